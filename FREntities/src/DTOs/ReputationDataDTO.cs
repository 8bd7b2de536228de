/*
 * Carries a file's reputation verdict, with its classification, severity, confidence and risk, all
 * set through the constructor. Because no Order is given, DataContractSerializer writes the
 * members in alphabetical order.
 */
using System.Runtime.Serialization;
using ReputationProvider.Entities.TC.Enum;

namespace FR.Entities.DTOs
{
    [DataContract(Name ="ReputationData", Namespace = "")]
    public class ReputationDataDTO
    {
        public ReputationDataDTO(FileClassification classification, Severity severity, Confidence confidence, double risk)
        {
            Classification = classification;
            Severity = severity;
            Confidence = confidence;
            Risk = risk;
        }

        [DataMember]
        public FileClassification Classification { get; set; }

        [DataMember]
        public Severity Severity { get; set; }

        [DataMember]
        public Confidence Confidence { get; set; }

        [DataMember]
        public double Risk { get; set; }
        
    }
}
