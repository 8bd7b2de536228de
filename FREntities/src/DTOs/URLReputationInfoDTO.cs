/*
 * Holds the reputation verdict for a URL as an XML data contract. The constructor creates the
 * phishing object and both category lists, so that Assign can write into them. Assign copies the
 * base fields and then the URL fields when the source is a URLReputationInfoDTO, and it builds new
 * collections instead of sharing the source's lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ValteTra.Helper;
using FR.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace FR.Entities.DTOs
{
    [DataContract(Name = "URLReputationInfo", Namespace = "")]
    public class URLReputationInfoDTO : ReputationInfoDTOBase
    {
        
        /// <summary>
        /// Each item is written as a GoogleCategory element in the empty namespace.
        /// </summary>
        [CollectionDataContract(Namespace = "", ItemName = "GoogleCategory")]
        public class GoogleSafeBrowsingCategoriesCollection : List<string>
        {
            
        }
        
        /// <summary>
        /// Each item is written as a MalwareType element.
        /// </summary>
        [CollectionDataContract(Namespace = "", ItemName = "MalwareType")]
        public class MalwareTypesCollection : List<string>
        {
            
        }

        public URLReputationInfoDTO(string resource)
            : base(resource)
        {
            Classification = URLClassification.Bad.GetEnumStringAttribute();
            Phishing = new URLPhishing();
            Categories = new List<URLFilterCategory>();
            GoogleSafeBrowsingCategories = new GoogleSafeBrowsingCategoriesCollection();
        }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Classification { get; set; }

        [DataMember(Order = 3)]
        public Severity Severity { get; set; }

        [DataMember(Order = 4)]
        public Confidence Confidence { get; set; }

        /// <summary>
        /// The initializers of -1 for Risk and VTPositives run only when the constructor runs.
        /// </summary>
        [DataMember(Order = 5)]
        public double Risk { get; set; } = -1;

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string MalwareFamily { get; set; }

        [DataMember(Order = 7)]
        public GoogleSafeBrowsingCategoriesCollection GoogleSafeBrowsingCategories { get; set; }

        [DataMember(Order = 8)]
        public URLPhishing Phishing { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public string ProtectionName { get; set; }

        /// <summary>
        /// Name changes the XML element to URLFilterCategories, while code keeps the name
        /// Categories.
        /// </summary>
        [DataMember(Order = 10, Name = "URLFilterCategories")]
        public List<URLFilterCategory> Categories { get; set; }

        [DataMember(Order = 11)]
        public int VTPositives { get; set; } = -1;

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public override void Assign(ReputationInfoDTOBase other_)
        {
            base.Assign(other_);

            var other = other_ as URLReputationInfoDTO;

            if (other != null)
            {
                Classification = other.Classification;
                Severity = other.Severity;
                Confidence = other.Confidence;
                Risk = other.Risk;
                MalwareFamily = other.MalwareFamily;

                // If the source collection is null, this object keeps its current collection
                // unchanged.
                if (other.GoogleSafeBrowsingCategories != null)
                {
                    // A new collection of the copied names, as for Categories below.
                    GoogleSafeBrowsingCategories = new GoogleSafeBrowsingCategoriesCollection();
                    GoogleSafeBrowsingCategories.AddRange(other.GoogleSafeBrowsingCategories);
                }

                ProtectionName = other.ProtectionName;

                // Brand and Type are copied into this object's existing URLPhishing, which the
                // constructor created.
                Phishing.Brand = other.Phishing.Brand;
                Phishing.Type = other.Phishing.Type;

                VTPositives = other.VTPositives;

                // Replaces the whole list with new URLFilterCategory objects that carry ID and
                // Name. For example, a source with two categories leaves exactly two new entries
                // here.
                Categories = new List<URLFilterCategory>();
                other.Categories.ForEach(
                    category => Categories.Add(new URLFilterCategory() {ID = category.ID, Name = category.Name}));
            }
        }
    }
}
