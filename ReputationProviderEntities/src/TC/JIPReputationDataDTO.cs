/*
 * IP reputation verdict with IP classification, severity, confidence and risk; its one constructor
 * needs all four values.
 */
using Newtonsoft.Json;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.Entities.TC

{
    public class JIPReputationDataDTO : JRepObject, System.IEquatable<JReputationDataDTO>
    {
        public IPClassification Classification { get; set; }

        public Severity Severity { get; set; }

        public Confidence Confidence { get; set; }

        public double Risk { get; set; }

        public JIPReputationDataDTO(IPClassification classification, Severity severity, Confidence confidence, double risk)
        {
            this.Classification = classification;
            this.Severity = severity;
            this.Confidence = confidence;
            this.Risk = risk;
        }
        /// <summary>
        /// Compares against a file verdict, JReputationDataDTO: false for null, else severity,
        /// confidence and exact risk must match; classification is not compared.
        /// </summary>
        public bool Equals(JReputationDataDTO other)
        {
            return other != null
                && this.Severity == other.Severity
                && this.Confidence == other.Confidence
                && this.Risk == other.Risk;
        }
    }
}
